/*
 * Possible results of a login attempt, including throttling and an unconfigured password.
 */
namespace FileServer.Core.Security;

public enum LoginOutcome
{
    Success,
    Rejected,
    Throttled,
    NotConfigured
}
