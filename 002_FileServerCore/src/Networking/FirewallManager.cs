namespace FileServer.Core.Networking;

public sealed record FirewallResult(bool Success, string Message)
{
    public static FirewallResult Ok(string message) => new(true, message);
    public static FirewallResult Fail(string message) => new(false, message);
}

// SKELETON: compiles only; the firewall issue fills it in.
public sealed class FirewallManager
{
    public static bool IsElevated => false;
    public Task<FirewallResult> EnsureRuleAsync(int port, CancellationToken cancellationToken) =>
        Task.FromResult(FirewallResult.Fail("not implemented"));
    public Task<FirewallResult> RemoveRuleAsync(int port, CancellationToken cancellationToken) =>
        Task.FromResult(FirewallResult.Fail("not implemented"));
}
