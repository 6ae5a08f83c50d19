/*
 * Carries how one login attempt ended as a single value. Each factory fills only the fields its
 * outcome uses; Token stays null and the spans stay zero otherwise.
 */
namespace FileServer.Core.Security;

/// <summary>How an attempt at <c>POST /api/auth/login</c> ended.</summary>
public readonly record struct LoginResult(LoginOutcome Outcome, string? Token, TimeSpan Lifetime, TimeSpan RetryAfter)
{
    public static LoginResult Success(string token, TimeSpan lifetime) => new(LoginOutcome.Success, token, lifetime, TimeSpan.Zero);

    public static LoginResult Rejected() => new(LoginOutcome.Rejected, null, TimeSpan.Zero, TimeSpan.Zero);

    /// <summary>
    /// RetryAfter is non-zero only for this outcome.
    /// </summary>
    public static LoginResult Throttled(TimeSpan retryAfter) => new(LoginOutcome.Throttled, null, TimeSpan.Zero, retryAfter);

    public static LoginResult NotConfigured() => new(LoginOutcome.NotConfigured, null, TimeSpan.Zero, TimeSpan.Zero);
}
