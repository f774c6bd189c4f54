/*
 * Defines the data records and the contract a launcher uses with an account service: begin a login
 * attempt, redeem it with a verifier, refresh or log out sessions, and record license acceptance.
 * Failures surface as AccountException carrying a code string. Optional operations have default
 * bodies, so an implementation supplying only the core calls still compiles.
 */
using System.Security.Cryptography;

namespace Parasites.Accounts;

public sealed record LoginAttemptInfo(string AttemptId, string BrowserUrl, DateTimeOffset ExpiresAt);

public sealed record LoginPoll(
    string Status,
    ClientSession? Session = null,
    string? Error = null);

public sealed record LicenseSubmission(
    string DocumentVersion,
    string DocumentSha256,
    string DocumentLanguage,
    DateTimeOffset ClientAcceptedAtUtc,
    string Method,
    string AppVersion,
    string InterfaceLanguage);

public sealed record LicenseRegistration(
    string UserId,
    string RecordId,
    DateTimeOffset ReceivedAtUtc,
    string DocumentVersion,
    string DocumentSha256);

public sealed record PublishedLicenseDocument(
    string Version,
    string Sha256,
    string Language,
    string ContentBase64);

public sealed class AccountException : Exception
{
    /// <summary>
    /// The message is always the same generic text, so callers must branch on Code to tell failures
    /// apart.
    /// </summary>
    public AccountException(string code) : base("Account operation failed.")
    {
        Code = code;
    }
    public string Code { get; }
}
public interface ILauncherAccountApi
{
    Task<LoginAttemptInfo> BeginAsync(string challenge, CancellationToken ct);
    Task<LoginPoll> RedeemAsync(
        string attemptId,
        string verifier,
        CancellationToken ct);
    Task<ClientSession> RefreshAsync(string refreshToken, CancellationToken ct);
    public bool SupportsRecoverableRefresh => false;
    /// <summary>
    /// By default this ignores attemptId and calls the two-argument overload, consistent with
    /// SupportsRecoverableRefresh returning false.
    /// </summary>
    public Task<ClientSession> RefreshAsync(
        string refreshToken,
        string? attemptId,
        CancellationToken ct) => RefreshAsync(refreshToken, ct);
    Task<AccountInfo> AccountAsync(string accessToken, CancellationToken ct);
    Task LogoutAsync(string accessToken, CancellationToken ct);
    /// <summary>
    /// Unless an implementation overrides it, this and both license calls below throw
    /// AccountException with code not_supported.
    /// </summary>
    public Task LogoutAllAsync(string accessToken, CancellationToken ct)
        => throw new AccountException("not_supported");
    public Task<LicenseRegistration> RecordLicenseAsync(
        string accessToken,
        LicenseSubmission receipt,
        CancellationToken ct)
        => throw new AccountException("not_supported");

    public Task<PublishedLicenseDocument> LicenseDocumentAsync(CancellationToken ct)
        => throw new AccountException("not_supported");
}
