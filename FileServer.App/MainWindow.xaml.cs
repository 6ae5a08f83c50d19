/*
 * A WPF window that edits, validates and applies a media file server's settings, starts and stops
 * that server, shows its status and log, manages shared folders, and finds, downloads or probes
 * ffmpeg. LoadSettingsIntoUi copies the host's settings object into the controls. CollectSettings
 * validates the controls and writes them back into that same object, and callers then pass it to
 * the host's ApplySettings. Host log and status events are marshalled onto the UI thread with
 * Dispatcher.Invoke. The _busy flag blocks a second start or stop while one is running. Closing
 * the window can be turned into hiding it to the tray.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using FileServer.Core;
using FileServer.Core.Configuration;
using FileServer.Core.Media;
using FileServer.Core.Security;
using FileServer.Core.Networking;

namespace FileServer.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source of the settings object, server state, URLs and transcoder; this window changes
    /// _host.Settings in place rather than working on a copy.
    /// </summary>
    private readonly ServerHost _host;
    /// <summary>
    /// Rows bound to SharesGrid; adding or removing rows reaches the settings only when
    /// CollectSettings copies this list into settings.Shares.
    /// </summary>
    private readonly ObservableCollection<ShareDefinition> _shares = new();
    /// <summary>
    /// Full log text shown in LogBox; Append trims it from the front once it grows too long.
    /// </summary>
    private readonly System.Text.StringBuilder _log = new();
    /// <summary>
    /// Set by RunBusyAsync while a start or stop is awaited; OnStartStop ignores clicks while it is
    /// true.
    /// </summary>
    private bool _busy;

    /// <summary>Closing the window hides it to the tray instead when tray mode is on.</summary>
    public bool HideInsteadOfClose { get; set; } = true;

    /// <summary>
    /// InitializeComponent must run before any control is touched. The grid's source is set before
    /// LoadSettingsIntoUi fills _shares, and the combos are filled before SelectOption picks stored
    /// values. The ffmpeg status check is started without being awaited, because a constructor
    /// cannot await.
    /// </summary>
    public MainWindow(ServerHost host)
    {
        _host = host;
        InitializeComponent();

        SharesGrid.ItemsSource = _shares;
        PopulateCombos();
        LoadSettingsIntoUi();

        _host.LogMessage += OnLogMessage;
        _host.StatusChanged += OnStatusChanged;
        UpdateStatusUi("Stopped", "The server is not listening.");
        RefreshFfmpegStatusAsync();
    }

    /// <summary>
    /// Raised by HideToTray just after the window hides, from the tray button or from a close that
    /// was turned into a hide.
    /// </summary>
    public event Action? HiddenToTray;

    // ------------------------------------------------------------------
    // Loading settings into the UI
    // ------------------------------------------------------------------

    private void PopulateCombos()
    {
        // The first argument is the value stored in settings and matched by SelectOption ignoring
        // case; the second is the label the combo shows through ComboOption.ToString.
        HardwareCombo.Items.Add(new ComboOption("auto", "Automatic (best available)"));
        HardwareCombo.Items.Add(new ComboOption("nvenc", "NVIDIA NVENC"));
        HardwareCombo.Items.Add(new ComboOption("qsv", "Intel Quick Sync"));
        HardwareCombo.Items.Add(new ComboOption("amf", "AMD AMF"));
        HardwareCombo.Items.Add(new ComboOption("software", "Software (CPU only)"));

        CodecCombo.Items.Add(new ComboOption("h264", "H.264 (compatible)"));
        CodecCombo.Items.Add(new ComboOption("hevc", "HEVC (smaller)"));

        // The order of QualityPresets.All sets the combo order, and so which preset is index 0,
        // the fallback in SelectOption.
        foreach (var preset in QualityPresets.All)
        {
            QualityCombo.Items.Add(new ComboOption(preset.Id, preset.DisplayName));
        }
    }

    /// <summary>
    /// Overwrites every control from _host.Settings. _shares is cleared first, so a second call
    /// would not duplicate rows.
    /// </summary>
    private void LoadSettingsIntoUi()
    {
        var settings = _host.Settings;

        _shares.Clear();
        foreach (var share in settings.Shares)
        {
            _shares.Add(share);
        }

        ServerNameBox.Text = settings.ServerName;
        // Numbers are written as plain integers, which CollectSettings reads back with
        // int.TryParse.
        SessionBox.Text = settings.SessionLifetimeHours.ToString(CultureInfo.InvariantCulture);
        FirewallCheck.IsChecked = settings.EnableFirewallRule;
        WriteCheck.IsChecked = settings.AllowWrite;
        MdnsCheck.IsChecked = settings.EnableMdns;

        HttpsEnabledCheck.IsChecked = settings.Https.Enabled;
        HttpsPortBox.Text = settings.Https.Port.ToString(CultureInfo.InvariantCulture);
        HttpsUpnpCheck.IsChecked = settings.Https.EnableUpnp;

        HttpEnabledCheck.IsChecked = settings.Http.Enabled;
        HttpPortBox.Text = settings.Http.Port.ToString(CultureInfo.InvariantCulture);
        HttpUpnpCheck.IsChecked = settings.Http.EnableUpnp;

        CertPathBox.Text = settings.Tls.CertificatePath;
        CertPasswordBox.Password = settings.Tls.CertificatePassword;
        // Runs after both enable checkboxes are set, so each panel's enabled state matches its
        // checkbox.
        SyncEndpointPanels();

        AutoStartCheck.IsChecked = settings.AutoStartServer;
        StartMinimisedCheck.IsChecked = settings.StartMinimisedToTray;
        CloseToTrayCheck.IsChecked = settings.MinimiseToTrayOnClose;

        FfmpegBox.Text = settings.Transcode.FfmpegPath;
        ConcurrencyBox.Text = settings.Transcode.MaxConcurrentTranscodes.ToString(CultureInfo.InvariantCulture);
        SegmentBox.Text = settings.Transcode.SegmentSeconds.ToString(CultureInfo.InvariantCulture);
        ThumbnailCacheBox.Text = settings.Transcode.ThumbnailCacheMaxMegabytes.ToString(CultureInfo.InvariantCulture);
        ThumbnailAgeBox.Text = settings.Transcode.ThumbnailCacheMaxAgeDays.ToString(CultureInfo.InvariantCulture);

        // A stored value that matches no option leaves the first option selected.
        SelectOption(HardwareCombo, settings.Transcode.PreferredHardware);
        SelectOption(CodecCombo, settings.Transcode.PreferredCodec);
        SelectOption(QualityCombo, settings.Transcode.DefaultQuality);

        // The password box is never filled with the stored secret; only the hint changes,
        // depending on whether a hash already exists.
        PasswordHint.Text = string.IsNullOrEmpty(settings.PasswordHash)
            ? "No password is set yet. The server will not start until you set one."
            : "Leave blank to keep the current password.";

        UrlList.ItemsSource = _host.Urls();
    }

    /// <summary>
    /// Selects the first option whose value equals the given one, ignoring case. A stored "NVENC"
    /// selects the nvenc option; an unknown value such as "xyz" selects index 0, which is "auto"
    /// for the hardware combo. An empty combo is left unchanged.
    /// </summary>
    private static void SelectOption(ComboBox combo, string value)
    {
        foreach (var item in combo.Items.Cast<ComboOption>())
        {
            if (item.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Reads the UI back into settings. Returns null on success, or a human readable reason
    /// when something is invalid.
    /// </summary>
    private string? CollectSettings()
    {
        // All early returns below happen before any field is written, except a failing password
        // check, so an invalid form leaves the settings untouched. The password block is the first
        // write.
        var settings = _host.Settings;

        // IsChecked is a nullable bool, so comparing with true treats an indeterminate box as off.
        var httpsWanted = HttpsEnabledCheck.IsChecked == true;
        var httpWanted = HttpEnabledCheck.IsChecked == true;
        if (!httpsWanted && !httpWanted)
        {
            return "Enable HTTPS or HTTP; the server needs at least one listener.";
        }

        // For a disabled listener, bad text is replaced by a default port rather than reported, so
        // a disabled endpoint still stores a valid port.
        var httpsProblem = ValidatePort(HttpsPortBox.Text, "HTTPS", httpsWanted, out var httpsPort);
        if (httpsProblem is not null) return httpsProblem;
        var httpProblem = ValidatePort(HttpPortBox.Text, "HTTP", httpWanted, out var httpPort);
        if (httpProblem is not null) return httpProblem;
        // Port clashes are only checked when both listeners are enabled; both boxes holding 8443
        // passes when HTTP is off.
        if (httpsWanted && httpWanted && httpsPort == httpPort)
        {
            return "HTTPS and HTTP must use different ports.";
        }

        // Ranges are inclusive: "720" is accepted, while "0", "721" or "abc" are rejected.
        if (!int.TryParse(SessionBox.Text, out var hours) || hours is < 1 or > 720)
        {
            return "Session length must be between 1 and 720 hours.";
        }
        if (!int.TryParse(ConcurrencyBox.Text, out var concurrency) || concurrency is < 1 or > 16)
        {
            return "Maximum simultaneous transcodes must be between 1 and 16.";
        }
        if (!int.TryParse(SegmentBox.Text, out var segment) || segment is < 2 or > 10)
        {
            return "Segment length must be between 2 and 10 seconds.";
        }
        if (!int.TryParse(ThumbnailCacheBox.Text, out var thumbnailCache) || thumbnailCache is < 32 or > 16384)
        {
            return "Thumbnail cache size must be between 32 and 16384 MB.";
        }
        if (!int.TryParse(ThumbnailAgeBox.Text, out var thumbnailAge) || thumbnailAge is < 1 or > 3650)
        {
            return "Thumbnail cache age must be between 1 and 3650 days.";
        }

        // Counts an endpoint as exposed only when it is both enabled and set to UPnP. The result
        // is passed to PasswordHasher.Validate, so its checks can depend on internet exposure.
        var internetExposed = (httpsWanted && HttpsUpnpCheck.IsChecked == true)
            || (httpWanted && HttpUpnpCheck.IsChecked == true);

        // A new password: hash it, replace the key, and retire old tokens.
        var password = PasswordBox.Password;
        // An empty box keeps the existing hash; if there is none, the form is refused further
        // down.
        if (!string.IsNullOrEmpty(password))
        {
            var problem = PasswordHasher.Validate(password, internetExposed);
            if (problem is not null)
            {
                return problem;
            }
            settings.PasswordHash = PasswordHasher.Hash(password);
            settings.TokenSigningKey = TokenService.NewSigningKey();
            // Clearing the box stops a second Apply from hashing the same password again and
            // rotating the signing key once more, which would sign sessions out again.
            PasswordBox.Clear();
            PasswordHint.Text = "Password updated. Existing sessions have been signed out.";
        }
        else if (string.IsNullOrEmpty(settings.PasswordHash))
        {
            return "Set a shared password before starting the server.";
        }
        // Runs on every successful path, whether or not the password changed.
        settings.EnsureValidTokenSigningKey();

        // A blank name falls back to the built-in name; any other name is stored trimmed.
        settings.ServerName = string.IsNullOrWhiteSpace(ServerNameBox.Text) ? "Gloss Media Server" : ServerNameBox.Text.Trim();
        settings.SessionLifetimeHours = hours;
        settings.EnableFirewallRule = FirewallCheck.IsChecked == true;
        settings.AllowWrite = WriteCheck.IsChecked == true;
        settings.EnableMdns = MdnsCheck.IsChecked == true;

        settings.Https.Enabled = httpsWanted;
        settings.Https.Port = httpsPort;
        // UPnP is stored as off for a disabled endpoint even when its box is still checked.
        settings.Https.EnableUpnp = httpsWanted && HttpsUpnpCheck.IsChecked == true;
        settings.Http.Enabled = httpWanted;
        settings.Http.Port = httpPort;
        settings.Http.EnableUpnp = httpWanted && HttpUpnpCheck.IsChecked == true;

        settings.Tls.CertificatePath = CertPathBox.Text.Trim();
        settings.Tls.CertificatePassword = CertPasswordBox.Password;

        settings.AutoStartServer = AutoStartCheck.IsChecked == true;
        settings.StartMinimisedToTray = StartMinimisedCheck.IsChecked == true;
        settings.MinimiseToTrayOnClose = CloseToTrayCheck.IsChecked == true;

        // Copies the current rows, so later additions or removals in the grid are not seen until
        // the next CollectSettings.
        settings.Shares = _shares.ToList();

        // Values from before the update, compared after the transcode fields are overwritten.
        var previousHardware = settings.Transcode.PreferredHardware;
        var previousCodec = settings.Transcode.PreferredCodec;
        var previousFfmpeg = settings.Transcode.FfmpegPath;
        settings.Transcode.FfmpegPath = FfmpegBox.Text.Trim();
        // The ffprobe path follows the ffmpeg folder: "C:\tools\ffmpeg.exe" gives
        // "C:\tools\ffprobe.exe".
        settings.Transcode.FfprobePath = DeriveFfprobePath(FfmpegBox.Text.Trim());
        settings.Transcode.MaxConcurrentTranscodes = concurrency;
        settings.Transcode.SegmentSeconds = segment;
        settings.Transcode.ThumbnailCacheMaxMegabytes = thumbnailCache;
        settings.Transcode.ThumbnailCacheMaxAgeDays = thumbnailAge;
        // SelectedValue is null when nothing is selected, so each combo falls back to a fixed
        // default.
        settings.Transcode.PreferredHardware = SelectedValue(HardwareCombo) ?? "auto";
        settings.Transcode.PreferredCodec = SelectedValue(CodecCombo) ?? "h264";
        settings.Transcode.DefaultQuality = SelectedValue(QualityCombo) ?? QualityPresets.DefaultId;

        // A changed encoder preference invalidates the cached probe result.
        if (previousHardware != settings.Transcode.PreferredHardware
            || previousCodec != settings.Transcode.PreferredCodec
            || !string.Equals(previousFfmpeg, settings.Transcode.FfmpegPath, StringComparison.OrdinalIgnoreCase))
        {
            // Both cached values are cleared together. Hardware and codec are compared exactly,
            // while the ffmpeg path is compared ignoring case.
            settings.Transcode.CachedEncoder = null;
            settings.Transcode.CachedEncoderMaxHeight = null;
        }

        return null;
    }

    /// <summary>
    /// A blank path, or a bare file name such as "ffmpeg.exe" that has no directory part, yields an
    /// empty string.
    /// </summary>
    private static string DeriveFfprobePath(string ffmpegPath)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return "";
        }
        var directory = Path.GetDirectoryName(ffmpegPath);
        return string.IsNullOrEmpty(directory) ? "" : Path.Combine(directory, "ffprobe.exe");
    }

    /// <summary>
    /// Null when the combo has no selection or holds an item that is not a ComboOption.
    /// </summary>
    private static string? SelectedValue(ComboBox combo)
        => (combo.SelectedItem as ComboOption)?.Value;

    /// <summary>
    /// Invalid input shows a warning and applies nothing. On success it applies the edited
    /// settings, refreshes the URL list and then re-checks ffmpeg.
    /// </summary>
    private async void OnApply(object sender, RoutedEventArgs e)
    {
        var problem = CollectSettings();
        if (problem is not null)
        {
            System.Windows.MessageBox.Show(this, problem, "Check the settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _host.ApplySettings(_host.Settings);
        Append("Settings saved.");
        UrlList.ItemsSource = _host.Urls();
        await RefreshFfmpegStatusAsync();
    }

    // ------------------------------------------------------------------
    // Start / stop
    // ------------------------------------------------------------------

    private async void OnStartStop(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a start or stop is still being awaited.
        if (_busy)
        {
            return;
        }

        // Stopping skips validation, so a half-edited form never blocks a stop.
        if (_host.State == ServerState.Running)
        {
            await RunBusyAsync("Stopping...", async () => await _host.StopAsync());
            return;
        }

        var problem = CollectSettings();
        if (problem is not null)
        {
            System.Windows.MessageBox.Show(this, problem, "Cannot start", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Settings are applied before the UPnP prompt, so declining keeps the new settings but
        // does not start the server.
        _host.ApplySettings(_host.Settings);

        // Lists only enabled endpoints with UPnP on. With HTTPS on 8443 and HTTP on 8420 both
        // forwarded, the text reads "HTTPS port 8443 and HTTP port 8420".
        var exposedEndpoints = _host.Settings.EnabledEndpoints.Where(endpoint => endpoint.Endpoint.EnableUpnp).ToList();
        if (exposedEndpoints.Count > 0)
        {
            var forwardedPorts = string.Join(" and ", exposedEndpoints.Select(endpoint => $"{endpoint.Scheme.ToUpperInvariant()} port {endpoint.Endpoint.Port}"));
            var unencrypted = exposedEndpoints.Any(endpoint => endpoint.Scheme == "http")
                ? "\n\nWARNING: one of these is the unencrypted HTTP port. The shared password and every file transferred over it will be readable by anything on the network path.\n\n"
                : "\n\nThe public mapping is HTTPS-only; verify the certificate fingerprint on every pinned client.\n\n";
            // No is the default button, so pressing Enter does not consent to exposure.
            var consent = System.Windows.MessageBox.Show(
                this,
                $"This will ask your router to forward {forwardedPorts} to this machine, making the server reachable from the internet."
                + "\n\nAnyone who guesses the shared password will be able to read every shared folder, and internet clients can attempt to sign in."
                + unencrypted
                + "Continue?",
                "Expose this server to the internet?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (consent != MessageBoxResult.Yes)
            {
                return;
            }
        }

        await RunBusyAsync("Starting...", async () => await _host.StartAsync());
        // StartAsync can end Faulted without throwing. The message shown is the last non-blank
        // status message that OnStatusChanged recorded.
        if (_host.State == ServerState.Faulted)
        {
            System.Windows.MessageBox.Show(this, _lastStatusMessage, "The server could not start", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Disables the button and shows the label while the action runs. Exceptions are logged and
    /// shown here rather than escaping the async void callers. The finally block always clears
    /// _busy and restores the button from the host state.
    /// </summary>
    private async Task RunBusyAsync(string label, Func<Task> action)
    {
        _busy = true;
        StartStopButton.IsEnabled = false;
        StartStopButton.Content = label;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            Append($"Error: {exception.Message}");
            System.Windows.MessageBox.Show(this, exception.Message, "Server error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            StartStopButton.IsEnabled = true;
            SyncStartStopButton();
        }
    }

    /// <summary>
    /// The label and the Open button follow the host's state, not the _busy flag.
    /// </summary>
    private void SyncStartStopButton()
    {
        var running = _host.State == ServerState.Running;
        StartStopButton.Content = running ? "Stop server" : "Start server";
        OpenButton.IsEnabled = running;
    }

    // ------------------------------------------------------------------
    // Status
    // ------------------------------------------------------------------

    private string _lastStatusMessage = "";

    /// <summary>
    /// Host status events are marshalled with a synchronous Invoke. A blank message does not
    /// overwrite the last stored one. While running, the detail line shows at most three URLs
    /// separated by spaces; otherwise it shows the message.
    /// </summary>
    private void OnStatusChanged(ServerStatus status)
    {
        Dispatcher.Invoke(() =>
        {
            if (!string.IsNullOrWhiteSpace(status.Message))
            {
                _lastStatusMessage = status.Message;
            }
            var detail = status.State == ServerState.Running
                ? string.Join("    ", status.Urls.Take(3))
                : status.Message;
            // Faulted is labelled "Not running", and any state not listed is labelled "Stopped".
            var stateLabel = status.State switch
            {
                ServerState.Running => "Running",
                ServerState.Starting => "Starting",
                ServerState.Stopping => "Stopping",
                ServerState.Faulted => "Not running",
                _ => "Stopped"
            };

            UpdateStatusUi(stateLabel, detail);
            UrlList.ItemsSource = status.Urls;
            SyncStartStopButton();
        });
    }

    /// <summary>
    /// The dot colour comes from _host.State rather than from the label passed in, using the brush
    /// resources named Good, Bad and Muted.
    /// </summary>
    private void UpdateStatusUi(string state, string detail)
    {
        StatusText.Text = state;
        StatusDetail.Text = detail;
        StatusDot.Fill = _host.State switch
        {
            ServerState.Running => (Brush)FindResource("Good"),
            ServerState.Faulted => (Brush)FindResource("Bad"),
            _ => (Brush)FindResource("Muted")
        };
        // The footer shows the docs URL only while running, using the primary URL with "/meta"
        // appended.
        FooterHint.Text = _host.State == ServerState.Running
            ? $"Interface docs: {_host.PrimaryUrl()}/meta"
            : "";
    }

    private void OnOpenBrowser(object sender, RoutedEventArgs e)
    {
        TrayManager.OpenUrl(_host.PrimaryUrl());
    }

    private void OnEndpointToggled(object sender, RoutedEventArgs e)
    {
        SyncEndpointPanels();
    }

    /// <summary>
    /// The null checks let this run when a panel or checkbox field is not yet assigned.
    /// </summary>
    private void SyncEndpointPanels()
    {
        if (HttpsPanel is not null)
        {
            HttpsPanel.IsEnabled = HttpsEnabledCheck?.IsChecked == true;
        }
        if (HttpPanel is not null)
        {
            HttpPanel.IsEnabled = HttpEnabledCheck?.IsChecked == true;
        }
    }

    /// <summary>
    /// Prompts only when the box becomes checked. Declining unchecks it, and if that fires this
    /// handler again it returns at once because the box is no longer checked.
    /// </summary>
    private void OnHttpUpnpToggled(object sender, RoutedEventArgs e)
    {
        if (HttpUpnpCheck.IsChecked != true)
        {
            return;
        }
        var consent = System.Windows.MessageBox.Show(
            this,
            "Forwarding the unencrypted HTTP port makes it reachable from the internet.\n\nThe shared password and the contents of every file will cross the internet in readable form,"
            + " and anyone between the client and this machine can capture them.\n\nForward the HTTPS port instead unless you have a specific reason not to.\n\nForward the unencrypted port anyway?",
            "Expose an unencrypted port?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (consent != MessageBoxResult.Yes)
        {
            HttpUpnpCheck.IsChecked = false;
        }
    }

    /// <summary>
    /// Returns null with the port on success, or an error message. Bad text for a listener that is
    /// not required gives 8443 for "HTTPS" and 8420 for any other label. Ports below 1024 are
    /// refused only when required and not elevated, so "80" for an enabled HTTP listener without
    /// admin rights is an error, while the same text for a disabled one is stored as 80.
    /// </summary>
    private static string? ValidatePort(string text, string label, bool required, out int port)
    {
        port = 0;
        if (!int.TryParse(text, out var value) || value is < 1 or > 65535)
        {
            if (!required)
            {
                port = label == "HTTPS" ? 8443 : 8420;
                return null;
            }
            return $"The {label} port must be a number between 1 and 65535.";
        }
        if (required && value < 1024 && !FirewallManager.IsElevated)
        {
            return $"{label} ports below 1024 usually need the app to run as administrator. Pick a higher port.";
        }
        port = value;
        return null;
    }

    /// <summary>
    /// Only fills the path box; the file is not opened or checked here beyond existing.
    /// </summary>
    private void OnBrowseCertificate(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a PKCS#12 certificate",
            Filter = "Certificate with private key|*.pfx;*.p12|All files|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            CertPathBox.Text = dialog.FileName;
        }
    }

    // ------------------------------------------------------------------
    // Shares
    // ------------------------------------------------------------------

    private void OnAddShare(object sender, RoutedEventArgs e)
    {
        // The using statement disposes the WinForms folder dialog after use.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder to share",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var path = dialog.SelectedPath;
        // Duplicates are matched by exact path text ignoring case, so "C:\Media" and "C:\Media\"
        // count as different.
        if (_shares.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show(this, "That folder is already shared.", "Already shared", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The share name is the folder's last path segment; new shares start enabled and
        // read-only.
        _shares.Add(new ShareDefinition { Name = new DirectoryInfo(path).Name, Path = path, Enabled = true, AllowWrite = false });
        Append($"Added share: {path}");
    }

    /// <summary>
    /// Does nothing when no row is selected.
    /// </summary>
    private void OnRemoveShare(object sender, RoutedEventArgs e)
    {
        if (SharesGrid.SelectedItem is ShareDefinition share)
        {
            _shares.Remove(share);
            Append($"Removed share: {share.Path}");
        }
    }

    // ------------------------------------------------------------------
    // Transcoding
    // ------------------------------------------------------------------

    private async Task RefreshFfmpegStatusAsync()
    {
        // The box, not the saved settings, so a browsed or just-downloaded ffmpeg shows before Apply.
        var tools = await new FfmpegLocator().LocateAsync(new TranscodeSettings { FfmpegPath = FfmpegBox.Text.Trim() });
        // A null result means ffmpeg was not found. Download stays available either way, but
        // probing is enabled only when ffmpeg was found.
        if (tools is null)
        {
            FfmpegStatus.Text = "ffmpeg was not found. Video transcoding is disabled until it is installed. Press Download to fetch a build automatically.";
            DownloadFfmpegButton.IsEnabled = true;
            ProbeButton.IsEnabled = false;
            return;
        }
        FfmpegStatus.Text = $"Found: {tools.FfmpegPath}" + (string.IsNullOrEmpty(tools.Version) ? "" : $"\n{tools.Version}");
        DownloadFfmpegButton.IsEnabled = true;
        ProbeButton.IsEnabled = true;
    }

    private void OnBrowseFfmpeg(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Locate ffmpeg.exe",
            Filter = "ffmpeg|ffmpeg.exe|Executables|*.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            FfmpegBox.Text = dialog.FileName;
            // Started without being awaited, so the dialog handler returns while the check runs.
            RefreshFfmpegStatusAsync();
        }
    }

    /// <summary>
    /// Downloads a prebuilt Windows ffmpeg and points the server at it. The exact source is named
    /// in the confirmation so nothing is fetched silently or from an unknown place.
    /// </summary>
    private async void OnDownloadFfmpeg(object sender, RoutedEventArgs e)
    {
        var consent = System.Windows.MessageBox.Show(
            this,
            $"Download a prebuilt ffmpeg for Windows?\n\n" +
            $"Source: {FfmpegDownloader.SourceDescription}\n" +
            $"URL: {FfmpegDownloader.DownloadUrl}\n" +
            $"Size: {FfmpegDownloader.ApproximateSize}\n\n" +
            $"It will be installed to:\n{FfmpegLocator.ManagedDirectory}",
            "Download ffmpeg?",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question,
            MessageBoxResult.OK);
        if (consent != MessageBoxResult.OK)
        {
            return;
        }

        // Both buttons stay disabled during the download. Probe is re-enabled through
        // RefreshFfmpegStatusAsync, and Download in the finally block.
        DownloadFfmpegButton.IsEnabled = false;
        ProbeButton.IsEnabled = false;
        var progress = new Progress<DownloadProgress>(value =>
        {
            // Fraction is null when the total size is unknown. Bytes are divided down to whole
            // megabytes, so 5,500,000 bytes shows as 5 MB, and a fraction of 0.46 shows as about
            // 46%.
            FfmpegStatus.Text = value.Fraction is { } fraction
                ? $"{value.Stage}: {fraction:P0} ({value.BytesReceived / 1024 / 1024} MB)"
                : $"{value.Stage}...";
        });

        try
        {
            var downloader = new FfmpegDownloader();
            var installed = await downloader.DownloadAsync(progress);
            Append($"ffmpeg installed to {installed.FfmpegPath}");
            // Clears the explicit path, so the refresh below and the next CollectSettings pass an
            // empty ffmpeg path.
            FfmpegBox.Text = "";
            await RefreshFfmpegStatusAsync();
            System.Windows.MessageBox.Show(
                this,
                "ffmpeg installed. Run 'Detect hardware encoders' next.",
                "Done",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            Append($"ffmpeg download failed: {exception.Message}");
            // Sets the probe button from the ffmpeg already there; the failure is shown over it.
            await RefreshFfmpegStatusAsync();
            // Written after the refresh so the failure text replaces the found or not-found
            // message.
            FfmpegStatus.Text = $"Download failed: {exception.Message}";
            System.Windows.MessageBox.Show(this, exception.Message, "Download failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            DownloadFfmpegButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The form is applied only if it validates; otherwise the probe runs with the settings as they
    /// already were. A forced reprobe tests the encoders again, and the report is then shown and
    /// the settings saved.
    /// </summary>
    private async void OnProbeHardware(object sender, RoutedEventArgs e)
    {
        ProbeButton.IsEnabled = false;
        HardwareReport.Text = "Testing each encoder with a real encode. This takes a few seconds...";
        try
        {
            if (CollectSettings() is null)
            {
                _host.ApplySettings(_host.Settings);
            }

            var report = await _host.InitialiseTranscoderAsync(forceReprobe: true);
            if (report is null)
            {
                HardwareReport.Text = "ffmpeg is not available, so no encoders could be tested.";
                return;
            }

            var builder = new System.Text.StringBuilder();
            builder.AppendLine(report.Summary).AppendLine();
            foreach (var gpu in report.Gpus)
            {
                builder.AppendLine($"  adapter   {gpu.Name} ({gpu.Vendor})");
            }
            builder.AppendLine();
            // Working encoders come first, each group ordered from highest to lowest priority.
            foreach (var result in report.Encoders.OrderByDescending(r => r.Working).ThenByDescending(r => r.Encoder.Priority))
            {
                var status = result.Working ? "OK  " : "--  ";
                var detail = result.Working ? $"{result.TestDuration.TotalSeconds:F1}s" : result.FailureReason ?? "unavailable";
                // The ffmpeg encoder name is left-aligned in 14 characters so the detail column
                // lines up.
                builder.AppendLine($"  {status}{result.Encoder.FfmpegName,-14} {detail}");
            }
            var selected = _host.Transcoder.SelectedEncoder;
            builder.AppendLine();
            builder.AppendLine(selected is null
                ? "  No usable encoder was found."
                : $"  Selected: {selected.DisplayName} ({selected.FfmpegName}), ladder ceiling {_host.Transcoder.MaxLadderHeight}p");
            HardwareReport.Text = builder.ToString();

            // Saves the settings after the probe and its report succeed; a failure skips this and
            // shows the error instead.
            _host.SaveSettings();
        }
        catch (Exception exception)
        {
            HardwareReport.Text = $"Probe failed: {exception.Message}";
        }
        finally
        {
            ProbeButton.IsEnabled = true;
        }
    }

    // ------------------------------------------------------------------
    // Log
    // ------------------------------------------------------------------

    private void OnLogMessage(string message)
    {
        // Host log events are marshalled onto the UI thread before touching LogBox.
        Dispatcher.Invoke(() => Append(message));
    }

    /// <summary>
    /// Each line is prefixed with the local time. Past 200,000 characters, the oldest 100,000 are
    /// dropped, so 200,050 shrinks to 100,050, and the cut can fall mid-line. The whole buffer is
    /// then copied into the box, which scrolls to the end.
    /// </summary>
    private void Append(string message)
    {
        _log.AppendLine($"{DateTime.Now:HH:mm:ss}  {message}");
        if (_log.Length > 200_000)
        {
            _log.Remove(0, 100_000);
        }
        LogBox.Text = _log.ToString();
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Clears both the buffer and the box, so the next Append does not bring old lines back.
    /// </summary>
    private void OnClearLog(object sender, RoutedEventArgs e)
    {
        _log.Clear();
        LogBox.Clear();
    }

    private void OnMinimiseToTray(object sender, RoutedEventArgs e)
    {
        HideToTray();
    }

    /// <summary>
    /// ToString returns the label, which is the text the combo shows for each item.
    /// </summary>
    private sealed record ComboOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    // ------------------------------------------------------------------
    // Window behaviour
    // ------------------------------------------------------------------

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close is cancelled and turned into a hide only when both the property and the stored
        // setting are true. The stored setting changes only after CollectSettings, so an unapplied
        // checkbox change has no effect yet.
        if (HideInsteadOfClose && _host.Settings.MinimiseToTrayOnClose)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Hide keeps the window object alive, so it can be shown again later.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        HiddenToTray?.Invoke();
    }
}
