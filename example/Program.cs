// Starts the media server where the desktop app can't run, as App.StartUp does:
//   dotnet run --project example -- <settings.json> [new-password]
using FileServer.Core;
using FileServer.Core.Configuration;
using FileServer.Core.Media;
using FileServer.Core.Security;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <settings.json> [new-password]");
    return 2;
}

await using var host = new ServerHost(new SettingsStore(Path.GetFullPath(args[0])));
host.LogMessage += message => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");

if (args.Length == 2)
{
    // Stored as the Users tab stores a new password: a fresh signing key ends every old token.
    var settings = host.Settings;
    settings.PasswordHash = PasswordHasher.Hash(args[1]);
    settings.TokenSigningKey = TokenService.NewSigningKey();
    host.ApplySettings(settings);
}

TranscodeManager.CleanOrphanedScratch();
try { await host.InitialiseTranscoderAsync(); }
catch (Exception ex) { Console.WriteLine($"Transcoder initialisation failed: {ex.Message}"); }

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var termination = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });

// The host has already logged the reason; as App.StartServerAsync does, it is reported and the run ends.
try { await host.StartAsync(); }
catch (Exception ex)
{
    Console.Error.WriteLine($"The server could not be started: {ex.Message}");
    return 1;
}
foreach (string url in host.Urls()) Console.WriteLine(url);
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
return 0;
