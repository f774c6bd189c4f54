/*
 * Holds session tokens and expiry times.
 */
namespace Parasites.Accounts;

public sealed record ClientSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset ExpiresAt,
    string? RefreshAttemptId = null)
{
    /// <summary>
    /// Replaces generated ToString, which would print both tokens.
    /// </summary>
    public override string ToString() => "ClientSession [redacted]";
}
