/*
 * Records how far preparing an install got and why it failed: the last step, failure reason,
 * HTTP status, request ID, server error code, transport error and metadata byte counts. The
 * record is per asynchronous flow, so concurrent preparations do not mix, and Snapshot gives
 * the launcher what to show or log after a failure.
 */

namespace Parasites.PatchCore.Diagnostics;

public enum PreparationStep
{
    TransportStarted, IdentityVerificationStarted, CatalogMatchingStarted, VerifyManifest, ValidateSaveLayout, AuthorizeDownload,
    ReadInstallation, WriteTransaction
}

public enum FailureReason
{
    MetadataDeadlineExpired, GrantMissingBearer, GrantReleaseMismatch, GrantIdentityMismatch, GrantTokenInvalid, GrantExpiredOnArrival, GrantLifetimeExceeded
}

public enum MetadataEncoding { Identity, Brotli, Unsupported }

public sealed record PreparationRecord(PreparationStep? Step = null, FailureReason? Reason = null, int? Status = null, string? RequestId = null,
    bool ServerError = false, string? ServerCode = null, string? Transport = null, MetadataEncoding? Encoding = null, long? DeclaredLength = null,
    long EncodedBytes = 0, long DecodedBytes = 0);

public static class PreparationDiagnostic
{
    private static readonly AsyncLocal<StrongBox<PreparationRecord>> Current = new();
    private sealed class StrongBox<T>(T value) { public T Value = value; }
    private static void Update(Func<PreparationRecord, PreparationRecord> change) { var box = Current.Value ??= new(new()); box.Value = change(box.Value); }

    public static PreparationRecord Snapshot() => Current.Value?.Value ?? new();
    public static void Step(PreparationStep step) => Update(r => r with { Step = step });
    public static void Reason(FailureReason reason) => Update(r => r with { Reason = reason });
    public static void Response(int status, string? requestId) => Update(r => r with { Status = status, RequestId = requestId });
    public static void ServerError(string? code = null) => Update(r => r with { ServerError = true, ServerCode = code ?? r.ServerCode });
    public static void Transport(Exception error) => Update(r => r with { Transport = error.GetType().Name + (error.InnerException is { } inner ? "/" + inner.GetType().Name : "") });
    public static void Body(MetadataEncoding encoding, long? declaredLength) => Update(r => r with { Encoding = encoding, DeclaredLength = declaredLength });
    public static void Bytes(long encoded, long decoded) => Update(r => r with { EncodedBytes = encoded, DecodedBytes = decoded });
}
