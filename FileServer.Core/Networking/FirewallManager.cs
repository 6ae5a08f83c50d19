using System.ComponentModel;
using FileServer.Core.Media;

namespace FileServer.Core.Networking;

/// <summary>The outcome of a firewall change, with a message fit for the server log.</summary>
public sealed record FirewallResult(bool Success, string Message)
{
    public static FirewallResult Ok(string message) => new(true, message);
    public static FirewallResult Fail(string message) => new(false, message);
}

/// <summary>
/// Adds and removes the inbound Windows Firewall rule for a server port through
/// <c>netsh advfirewall firewall</c>. Failures are returned, never thrown, so the server goes on.
/// </summary>
public sealed class FirewallManager
{
    private static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether the process runs with administrator rights (an elevated token on Windows, the
    /// effective root user elsewhere), which adding a rule and binding a port below 1024 need.
    /// </summary>
    public static bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>Adds an inbound TCP allow rule for the port unless one with its name already exists.</summary>
    public async Task<FirewallResult> EnsureRuleAsync(int port, CancellationToken cancellationToken)
    {
        string name = RuleName(port);
        try
        {
            // netsh exits with 1 when no rule matches the name, with 0 when one does.
            if ((await NetshAsync(cancellationToken, "show", "rule", $"name={name}").ConfigureAwait(false)).Succeeded)
                return FirewallResult.Ok($"The Windows Firewall rule \"{name}\" already exists.");
            var added = await NetshAsync(cancellationToken, "add", "rule", $"name={name}", "dir=in", "action=allow",
                "protocol=TCP", $"localport={port}").ConfigureAwait(false);
            return added.Succeeded
                ? FirewallResult.Ok($"Added the Windows Firewall rule \"{name}\" for inbound TCP {port}.")
                : FirewallResult.Fail($"netsh could not add the rule \"{name}\": {Describe(added)}");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            return FirewallResult.Fail($"netsh could not be run: {ex.Message}");
        }
    }

    /// <summary>Deletes the port's rule; a rule that is not there counts as removed.</summary>
    public async Task<FirewallResult> RemoveRuleAsync(int port, CancellationToken cancellationToken)
    {
        string name = RuleName(port);
        try
        {
            // Asking first tells "no such rule" from a refusal by the exit code alone, whatever the
            // language of netsh's messages.
            if (!(await NetshAsync(cancellationToken, "show", "rule", $"name={name}").ConfigureAwait(false)).Succeeded)
                return FirewallResult.Ok($"There is no Windows Firewall rule \"{name}\".");
            var deleted = await NetshAsync(cancellationToken, "delete", "rule", $"name={name}").ConfigureAwait(false);
            return deleted.Succeeded
                ? FirewallResult.Ok($"Removed the Windows Firewall rule \"{name}\".")
                : FirewallResult.Fail($"netsh could not delete the rule \"{name}\": {Describe(deleted)}");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            return FirewallResult.Fail($"netsh could not be run: {ex.Message}");
        }
    }

    private static string RuleName(int port) => $"Gloss Media Server (TCP {port})";

    private static Task<ProcessResult> NetshAsync(CancellationToken cancellationToken, params string[] arguments) =>
        ProcessRunner.RunAsync("netsh", ["advfirewall", "firewall", .. arguments], RunTimeout, cancellationToken);

    /// <summary>netsh's own words on one line (it writes its errors to standard output), else the exit code.</summary>
    private static string Describe(ProcessResult result) => result.TimedOut
        ? "it did not answer in time."
        : string.Join(" ", $"{result.StandardOutput}\n{result.StandardError}".Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) is { Length: > 0 } text
            ? text : $"exit code {result.ExitCode}.";
}
