/*
 * Runs the embedded web server through its whole life: the constructor loads saved settings into
 * the share registry, authentication and video library, and `StartAsync` checks the shares and
 * auth, builds a Kestrel application with its listeners, static client and discovered route
 * modules, then applies mDNS, firewall and router mappings. `StopAsync` undoes this in reverse and
 * disposes the application. Both run one at a time behind a single gate. Every state change goes
 * through `SetState`, which logs and raises `StatusChanged` with a fresh URL list. `_app`,
 * `_context` and `_certificate` are filled by a start and cleared by a stop or a failed start.
 */
using System.Net;
using System.Reflection;
using FileServer.Core.Configuration;
using FileServer.Core.Diagnostics;
using FileServer.Core.Endpoints;
using FileServer.Core.Media;
using FileServer.Core.Networking;
using FileServer.Core.Security;
using FileServer.Core.Shares;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography.X509Certificates;

namespace FileServer.Core;

/// <summary>
/// Owns the embedded ASP.NET Core host and the end-to-end server lifecycle.
/// </summary>
public sealed class ServerHost : IAsyncDisposable
{
    private readonly SettingsStore _store;
    /// <summary>
    /// These managers are created once per host and survive every stop and restart; each
    /// `BuildApplication` hands the same instances to a new `ServerContext`, and only
    /// `DisposeAsync` releases them.
    /// </summary>
    private readonly ShareRegistry _shares = new();
    private readonly AuthService _auth = new();
    private readonly VideoLibrary _library;
    private readonly TranscodeManager _transcoder = new();
    private readonly StreamingMonitor _streamingMonitor = new();
    private readonly UpnpManager _httpUpnp = new();
    private readonly UpnpManager _httpsUpnp = new();
    private readonly FirewallManager _firewall = new();
    private readonly MdnsAdvertiser _mdns = new();
    /// <summary>
    /// A one-slot semaphore that serialises `StartAsync` and `StopAsync`; `DisposeAsync` goes
    /// through `StopAsync`, so it waits its turn as well.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    /// <summary>
    /// Set by `BuildApplication` and cleared by `DisposeApplicationAsync`, so they are non-null
    /// only between a build and the next teardown.
    /// </summary>
    private WebApplication? _app;
    private ServerContext? _context;
    private ServerSettings _settings;

    public ServerHost(SettingsStore? store = null)
    {
        _store = store ?? new SettingsStore();
        // Settings are loaded first because the share registry and auth setup on the next lines
        // are configured from them.
        _settings = _store.Load();
        _shares.Replace(_settings.Shares, _settings.AllowWrite);
        _auth.Configure(_settings);
        // The library is built over the live share registry; `ApplySettings` invalidates it rather
        // than building a new one.
        _library = new VideoLibrary(_shares);
        // HTTP and HTTPS each have their own `UpnpManager`, and the label tells their log lines
        // apart.
        _httpUpnp.StatusChanged += status => OnUpnpStatusChanged("HTTP", status);
        _httpsUpnp.StatusChanged += status => OnUpnpStatusChanged("HTTPS", status);
    }

    /// <summary>
    /// Raises `StatusChanged` without changing `State`, using the router message as the status
    /// text; `CurrentStatus` rebuilds `Urls()`, so a new public mapping appears in the list at
    /// once.
    /// </summary>
    private void OnUpnpStatusChanged(string label, UpnpStatus status)
    {
        Log($"{label} port forwarding: {status.Message}");
        StatusChanged?.Invoke(CurrentStatus(status.Message));
    }

    public ServerState State { get; private set; }
    public ServerSettings Settings => _settings;
    public TranscodeManager Transcoder => _transcoder;
    public UpnpManager HttpUpnp => _httpUpnp;
    public UpnpManager HttpsUpnp => _httpsUpnp;
    public MdnsAdvertiser Mdns => _mdns;
    public ShareRegistry Shares => _shares;

    public event Action<string>? LogMessage;
    public event Action<ServerStatus>? StatusChanged;

    /// <summary>
    /// Shares, auth and the library pick up the new settings at once. Listener ports, the
    /// certificate and network exposure are read during `StartAsync`, so changes to those apply at
    /// the next start.
    /// </summary>
    public void ApplySettings(ServerSettings settings)
    {
        _settings = settings;
        _store.Save(settings);
        _shares.Replace(settings.Shares, settings.AllowWrite);
        _auth.Configure(settings);
        _library.Invalidate();
    }

    /// <summary>
    /// Writes the current settings object without the re-registration `ApplySettings` performs.
    /// </summary>
    public void SaveSettings() => _store.Save(_settings);

    public Task<HardwareReport> InitialiseTranscoderAsync(bool forceReprobe = false,
        CancellationToken cancellationToken = default)
    {
        // Transcoder progress text is routed into `Log`, so it reaches `LogMessage` subscribers.
        IProgress<string> progress = new Progress<string>(Log);
        return _transcoder.InitialiseAsync(_settings.Transcode, progress, forceReprobe, cancellationToken);
    }

    public async Task<ServerStatus> StartAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try block, so a cancelled wait neither releases a gate it
        // never took nor changes `State`.
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Starting, Stopping and Running all count as busy, so a second start never builds
            // another host while one is live or still being torn down. A Faulted or Stopped state
            // may start again.
            if (State is ServerState.Running or ServerState.Starting or ServerState.Stopping)
                return CurrentStatus("Server is already running.");

            // Listeners see `Starting` before any validation runs; a validation failure then moves
            // them to `Faulted`.
            SetState(ServerState.Starting, "Starting...");

            // Each check below throws, so the catch sets Faulted and disposes any host before the
            // exception reaches the caller.
            if (_shares.Enabled.Count == 0)
                throw new InvalidOperationException(
                    "No enabled share was found. Add and enable at least one folder on the Folders tab.");
            // Only the first missing folder is reported, even if several have vanished.
            if (_shares.Enabled.FirstOrDefault(share => !Directory.Exists(share.Path)) is { } missing)
                throw new DirectoryNotFoundException($"Shared folder no longer exists: {missing.Path}");
            if (_settings.BindsAllAddresses && _auth.IsDisabled)
            {
                throw new InvalidOperationException(
                    "Refusing to share the whole network with authentication disabled. Set a password on the " +
                    "Users tab before binding to all network interfaces.");
            }
            // Unlike the auth check above, plain HTTP on all interfaces only logs a warning and
            // start continues.
            if (_settings.BindsAllAddresses && !_settings.Https.Enabled)
            {
                Log("WARNING: the server is reachable from the network over unencrypted HTTP. Logins, session " +
                    "cookies and file contents can be read or modified by anyone able to observe the traffic. " +
                    "Turn on HTTPS (the default profile) unless this is a controlled network.");
            }

            // The public address is looked up only for a certificate the program resolves itself
            // (HTTPS on, no certificate path) on an all-interface bind. A failed lookup is logged
            // and start goes on without it.
            IPAddress? externalCertificateAddress = null;
            if (_settings.Https.Enabled && string.IsNullOrEmpty(_settings.Tls.CertificatePath) &&
                _settings.BindsAllAddresses)
            {
                externalCertificateAddress = await NetworkInfo.DetectExternalAddressAsync(
                    _settings.Upnp.ExternalAddressService, cancellationToken).ConfigureAwait(false);
                if (externalCertificateAddress == null)
                {
                    Log("Could not detect the public IP address. The certificate will cover local addresses " +
                        "and the stable host name; browsing through an external address will not match it.");
                }
                else
                {
                    Log($"Public address {externalCertificateAddress} will be added to the certificate.");
                }
            }

            // `_app` is assigned before it starts, so if `StartAsync` throws, the catch can still
            // dispose it. `BuildApplication` itself throws when HTTPS cannot get a certificate.
            _app = BuildApplication(externalCertificateAddress);
            await _app.StartAsync(cancellationToken).ConfigureAwait(false);

            // Runs only after Kestrel is listening. Any exception from mDNS, firewall or UPnP
            // lands in the catch below and faults the whole start.
            await ApplyNetworkExposureAsync(cancellationToken).ConfigureAwait(false);
            // The status is taken after SetState so the caller sees the Running state with the
            // message raised to listeners.
            SetState(ServerState.Running, "Running.");
            return CurrentStatus("Running.");
        }
        catch (Exception ex)
        {
            // `Faulted` is set before cleanup, and its message is the exception text.
            SetState(ServerState.Faulted, ex.Message);
            try
            {
                // A cleanup error is logged and swallowed so that the original start exception is
                // the one rethrown.
                await DisposeApplicationAsync().ConfigureAwait(false);
            }
            catch (Exception cleanupEx)
            {
                Log($"Error while cleaning up after a failed start: {cleanupEx.Message}");
            }
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<ServerStatus> StopAsync(CancellationToken cancellationToken = default)
    {
        // As in `StartAsync`, the gate is taken before the try, so a cancelled wait does not
        // release it.
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A Faulted server is not Stopped, so stop still runs the full cleanup after a failed
            // start.
            if (State == ServerState.Stopped)
                return CurrentStatus("Already stopped.");

            SetState(ServerState.Stopping, "Stopping...");

            // Teardown order is mDNS, the HTTPS then HTTP router mappings, transcode sessions,
            // then Kestrel. No record is kept of which steps a start completed, so all of them
            // run. Firewall rules stay in place; only `RemoveFirewallRuleAsync` removes them.
            _mdns.Stop();
            Log("Removing router port mappings...");
            await _httpsUpnp.UnmapPortAsync().ConfigureAwait(false);
            await _httpUpnp.UnmapPortAsync().ConfigureAwait(false);
            await _transcoder.ShutdownSessionsAsync().ConfigureAwait(false);

            if (_app != null)
            {
                try
                {
                    // The caller's token bounds graceful shutdown. A timeout or an already
                    // disposed host is ignored so that disposal and the `Stopped` state still
                    // follow.
                    await _app.StopAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                    // Graceful shutdown timed out or the host was already disposed.
                }
            }

            await DisposeApplicationAsync().ConfigureAwait(false);

            SetState(ServerState.Stopped, "Stopped.");
            return CurrentStatus("Stopped.");
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Each step runs only when its setting is on. Firewall and UPnP results are logged rather than
    /// thrown, but exceptions from these calls propagate to `StartAsync`.
    /// </summary>
    private async Task ApplyNetworkExposureAsync(CancellationToken cancellationToken)
    {
        if (_settings.EnableMdns)
        {
            // Transcoder readiness is sampled once at start, so an encoder that becomes ready
            // later is not reflected in this advertisement.
            string mdnsResult = _mdns.Start(_settings.ServerName, _settings.InstallationId,
                _settings.PrimaryPort, _settings.Https.Enabled,
                _transcoder.IsReady);
            Log(mdnsResult);
        }

        if (_settings.EnableFirewallRule)
        {
            Log("Checking the Windows Firewall rules...");
            foreach (var (scheme, endpoint) in _settings.EnabledEndpoints)
            {
                var result = await _firewall.EnsureRuleAsync(endpoint.Port, cancellationToken)
                    .ConfigureAwait(false);
                Log(result.Success ? $"{scheme.ToUpperInvariant()}: {result.Message}"
                    : $"Firewall ({scheme.ToUpperInvariant()}): {result.Message}");
            }
        }

        foreach (var (scheme, endpoint) in _settings.EnabledEndpoints)
        {
            if (!endpoint.EnableUpnp) continue;
            // Only the exact string "https" selects the HTTPS manager; every other scheme uses the
            // HTTP one.
            var manager = scheme == "https" ? _httpsUpnp : _httpUpnp;
            Log($"Asking the router to forward the {scheme.ToUpperInvariant()} port...");
            var status = await manager.MapPortAsync(endpoint.Port, _settings.InstallationId,
                cancellationToken).ConfigureAwait(false);
            // Only a confirmed mapping that comes with an external address is reported; a null or
            // unmapped status is skipped silently.
            if (status?.State == UpnpState.Mapped && status.ExternalAddress is { } external)
            {
                Log($"Router reports public mapping {scheme}://{external}:{status.ExternalPort}/ " +
                    $"to local TCP {endpoint.Port}. Verify this address from a different network; " +
                    "UPnP acceptance alone cannot prove internet reachability.");
                if (scheme == "http")
                {
                    Log("WARNING: the forwarded port serves cleartext HTTP. The shared password and every " +
                        "file transferred are readable by anything on the network path.");
                }
            }
        }
    }

    /// <summary>A concise, actionable reason playback is unavailable.</summary>
    public string DescribeTranscoderFailure()
    {
        // Causes are checked in order: no ffmpeg tools, no hardware report, no encoder that passed
        // its test. The preference-mismatch message is the fallback and is not checked here, so it
        // assumes the caller already knows playback failed.
        if (_transcoder.Tools == null)
            return "ffmpeg was not found, so video could not be prepared for streaming. " +
                   "Open the Video tab and press Download to install it, then run \"Detect hardware encoders\".";
        var report = _transcoder.Report;
        if (report == null)
            return "No video encoder has been selected yet. Open the Video tab and run \"Detect hardware encoders\".";
        if (!report.Working.Any())
            return "ffmpeg is installed but no video encoder on this machine passed its test. " +
                   "Open the Video tab, run \"Detect hardware encoders\" and check the report.";
        return $"No encoder matched the current preference ({_settings.Transcode.PreferredHardware} / " +
               $"{_settings.Transcode.PreferredCodec}). Open the Video tab, run " +
               "\"Detect hardware encoders\" and pick a combination the report lists as working.";
    }

    /// <summary>
    /// Both rules are removed by the configured port numbers, whether or not each endpoint is
    /// enabled. HTTPS goes first, and on failure the HTTPS message wins when both fail.
    /// </summary>
    public async Task<FirewallResult> RemoveFirewallRuleAsync(CancellationToken cancellationToken = default)
    {
        var https = await _firewall.RemoveRuleAsync(_settings.Https.Port, cancellationToken).ConfigureAwait(false);
        var http = await _firewall.RemoveRuleAsync(_settings.Http.Port, cancellationToken).ConfigureAwait(false);
        return https.Success && http.Success
            ? FirewallResult.Ok($"Removed the firewall rules for TCP {_settings.Https.Port} and {_settings.Http.Port}.")
            : FirewallResult.Fail(https.Success ? http.Message : https.Message);
    }

    private WebApplication BuildApplication(IPAddress? externalCertificateAddress)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Default log providers are dropped, and everything from Debug upward is forwarded into
        // `Log`, and from there to `LogMessage` subscribers.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Debug);
        builder.Logging.AddProvider(new ForwardingLoggerProvider(Log));
        builder.WebHost.ConfigureKestrel(options =>
        {
            // The Kestrel body cap is the upload limit plus 16 MiB (16,777,216 bytes). The extra
            // room covers multipart framing, while `MultipartBodyLengthLimit` below enforces the
            // upload size itself.
            options.Limits.MaxRequestBodySize = FileModule.MaxUploadBytes + 16 * 1024 * 1024;
        });

        // Must run before the `ServerContext` is built, because it sets `_certificate`, which the
        // initializer below reads.
        ConfigureListeners(builder, externalCertificateAddress);
        builder.Services.AddRouting();
        builder.Services.Configure<FormOptions>(options =>
        {
            options.MultipartBodyLengthLimit = FileModule.MaxUploadBytes;
            // Form sections over 64 KiB are buffered to disk instead of memory.
            options.MemoryBufferThreshold = 64 * 1024;
        });

        // Cleared on every build so that a restarted server begins with an empty monitor.
        _streamingMonitor.Clear();
        var context = new ServerContext
        {
            Settings = _settings,
            Shares = _shares,
            Auth = _auth,
            Transcoder = _transcoder,
            VideoLibrary = _library,
            StreamingMonitor = _streamingMonitor,
            HttpUpnp = _httpUpnp,
            HttpsUpnp = _httpsUpnp,
            Mdns = _mdns,
            Certificate = _certificate,
            StartedUtc = DateTimeOffset.UtcNow
        };
        builder.Services.AddSingleton(context);

        var app = builder.Build();
        // Middleware runs in registration order, so every request passes through `UsePlaybackCors`
        // and then `UseAuthenticationGate` before the static client or any module route.
        app.UsePlaybackCors();
        app.UseAuthenticationGate(context);
        MapStaticClient(app);
        var modules = DiscoverModules();
        foreach (IRouteModule module in modules)
        {
            module.MapRoutes(app, context);
            Log($"Mapped route module: {module.Name}");
        }
        // Modules are stored on the context only after all of them have mapped their routes.
        context.Modules = modules;
        _context = context;
        return app;
    }

    private X509Certificate2? _certificate;
    public string Scheme => _settings.PrimaryScheme;
    public X509Certificate2? Certificate => _certificate;

    private void ConfigureListeners(WebApplicationBuilder builder, IPAddress? externalCertificateAddress)
    {
        // Cleared first so that a start without HTTPS does not keep the previous run's
        // certificate.
        _certificate = null;
        // An unparseable bind address falls back to `IPAddress.Any`, the IPv4 wildcard.
        IPAddress bind = IPAddress.TryParse(_settings.BindAddress, out var parsed) ? parsed : IPAddress.Any;

        X509Certificate2? certificate = null;
        if (_settings.Https.Enabled)
        {
            var manager = new CertificateManager();
            // The certificate is asked to cover the detected public address, when there is one,
            // and the stable mDNS host name.
            certificate = manager.Resolve(_settings.Tls, out string certificateStatus,
                externalCertificateAddress is { } externalAddress ? [externalAddress] : null,
                [MdnsAdvertiser.GetStableHostName(_settings.InstallationId)]);
            // Throwing here faults `StartAsync` instead of silently serving HTTP only.
            if (certificate == null)
                throw new InvalidOperationException($"HTTPS could not start: {certificateStatus}");
            var description = CertificateManager.Describe(certificate);
            Log(description.SelfSigned
                ? $"Using a self-signed certificate ({description.Thumbprint[..12]}...), valid until " +
                  $"{description.NotAfter:d}. Clients will warn until it is trusted; download it from " +
                  "/api/tls/certificate."
                : $"Using certificate for {description.Subject}, valid until {description.NotAfter:d}.");
            _certificate = certificate;
        }

        // This second `ConfigureKestrel` callback is applied alongside the body-size one. HTTPS
        // listens only when a certificate was resolved, and both schemes use the same bind
        // address.
        builder.WebHost.ConfigureKestrel(options =>
        {
            if (_settings.Https.Enabled && certificate != null)
            {
                options.Listen(bind, _settings.Https.Port, listen => listen.UseHttps(certificate));
                Log($"Listening for HTTPS on port {_settings.Https.Port}.");
            }
            if (_settings.Http.Enabled)
            {
                options.Listen(bind, _settings.Http.Port);
                Log($"Listening for HTTP on port {_settings.Http.Port}.");
            }
        });
    }
    private static IReadOnlyList<IRouteModule> DiscoverModules()
    {
        List<IRouteModule> discovered = [];
        // The host assembly comes first, then every non-dynamic assembly loaded at this moment;
        // `Distinct` drops the repeated host entry. Assemblies not yet loaded contribute no
        // modules.
        Assembly[] assemblies = new[] { typeof(ServerHost).Assembly }
            .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            .Distinct()
            .ToArray();
        foreach (Assembly assembly in assemblies)
        {
            Type[] types;
            // A partial load keeps whichever types did load; a missing file or type-load failure
            // skips the whole assembly.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).Cast<Type>().ToArray(); }
            catch (Exception ex) when (ex is FileNotFoundException or TypeLoadException) { continue; }

            foreach (Type type in types)
            {
                // `GetConstructor(Type.EmptyTypes)` finds only a public parameterless instance
                // constructor, so a module needs one to be created.
                if (type.IsAbstract || type.IsInterface || type.GetConstructor(Type.EmptyTypes) == null) continue;
                // A type already instantiated is not added a second time.
                if (typeof(IRouteModule).IsAssignableFrom(type) &&
                    !discovered.Any(module => module.GetType() == type))
                {
                    if (Activator.CreateInstance(type) is IRouteModule module) discovered.Add(module);
                }
            }
        }

        // Sorted by `Order`, then by `Name` ordinally, so modules sharing an `Order` still map in
        // a fixed sequence.
        return discovered.OrderBy(module => module.Order).ThenBy(module => module.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Serves the browser client from its own directory.
    ///
    /// Every path is restricted to the embedded <c>wwwroot</c>: the configured share roots
    /// are never handed to <c>UseDefaultFiles</c>/<c>UseStaticFiles</c>, and
    /// <c>ServeUnknownFileTypes</c> stays off so files without a known content type are
    /// not served.
    /// </summary>
    private static void MapStaticClient(WebApplication app)
    {
        string clientRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // Without a `wwwroot` folder the server runs with API routes only, and no error is raised.
        if (!Directory.Exists(clientRoot)) return;

        var fileProvider = new PhysicalFileProvider(clientRoot);
        // `UseDefaultFiles` has to come before `UseStaticFiles`, because it only rewrites a folder
        // request to its default file and `UseStaticFiles` then serves that file.
        app.UseDefaultFiles(new DefaultFilesOptions
        {
            FileProvider = fileProvider,
            RequestPath = ""
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = fileProvider,
            RequestPath = "",
            ServeUnknownFileTypes = false
        });
    }

    /// <summary>
    /// Disposing the application also stops it. `_context` is dropped so that no stale context
    /// outlives its host.
    /// </summary>
    private async Task DisposeApplicationAsync()
    {
        if (_app != null)
        {
            await _app.DisposeAsync().ConfigureAwait(false);
            _app = null;
        }
        _context = null;
    }

    /// <summary>The primary browsable URL, using the primary local address.</summary>
    public string PrimaryUrl()
    {
        var address = NetworkInfo.GetPrimaryLocalAddress();
        return $"{_settings.PrimaryScheme}://{address}:{_settings.PrimaryPort}";
    }

    /// <summary>All browsable URLs: loopback, every local address, the advertised host name and a public router mapping.</summary>
    public IReadOnlyList<string> Urls()
    {
        // For each enabled endpoint the list gets localhost, every local address, the mDNS host
        // name while it is advertising, and a public router mapping. A mapping reporting a private
        // external address is left out, and `Distinct` removes repeats.
        var urls = new List<string>();
        var localAddresses = NetworkInfo.GetLocalAddresses();
        foreach (var (scheme, endpoint) in _settings.EnabledEndpoints)
        {
            urls.Add($"{scheme}://localhost:{endpoint.Port}");
            urls.AddRange(localAddresses.Select(address => $"{scheme}://{address}:{endpoint.Port}"));

            if (_mdns is { IsAdvertising: true, HostName: { } host })
                urls.Add($"{scheme}://{host}:{endpoint.Port}");

            UpnpStatus? mapping = scheme == "https" ? _httpsUpnp.Status : _httpUpnp.Status;
            if (mapping is { State: UpnpState.Mapped, ExternalAddress: { } external, ExternalPort: int externalPort }
                && !UpnpManager.IsPrivate(external))
            {
                urls.Add($"{scheme}://{external}:{externalPort}");
            }
        }
        return urls.Distinct().ToList();
    }

    /// <summary>
    /// `State` is set before the event, so handlers and the returned status both see the new state.
    /// </summary>
    private void SetState(ServerState state, string message)
    {
        State = state;
        Log(message);
        StatusChanged?.Invoke(CurrentStatus(message));
    }

    /// <summary>
    /// Builds the URL list anew on every call, so each status reflects the current network
    /// addresses and mappings.
    /// </summary>
    private ServerStatus CurrentStatus(string message) =>
        new(State, message, _settings.PrimaryPort, Urls());

    private void Log(string message) => LogMessage?.Invoke(message);

    public async ValueTask DisposeAsync()
    {
        // Stops first (only a status message when already stopped), then releases the managers.
        // The gate is disposed last, so the host cannot be started or stopped again after this.
        await StopAsync().ConfigureAwait(false);
        _mdns.Dispose();
        await _httpsUpnp.DisposeAsync().ConfigureAwait(false);
        await _httpUpnp.DisposeAsync().ConfigureAwait(false);
        await _transcoder.DisposeAsync().ConfigureAwait(false);
        _lifecycleGate.Dispose();
    }
}
