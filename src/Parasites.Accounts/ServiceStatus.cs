/*
 * Fetches a small JSON health report from a fixed HTTPS origin and accepts it only if it is
 * complete, consistent and recent. CheckAsync sends one uncached GET, reads at most 2,048 bytes
 * and checks the exact property set. It then feeds the response's Date and Age headers into
 * ServiceTimeProvider before judging freshness. That provider is exposed as Clock, so after a
 * well-formed response with a usable Date header, time is measured from the server's clock plus
 * locally elapsed ticks.
 */
namespace Parasites.Accounts;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

public sealed record ServiceStatusSnapshot(
    DateTimeOffset CheckedAt,
    string Api,
    string Catalog,
    string Storage)
{
    /// <summary>
    /// Lets the report time lead now by up to 60 seconds and trail it by up to 3 minutes; with now
    /// at 12:00:00, 12:00:50 and 11:57:00 pass while 12:01:01 and 11:56:59 fail.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) =>
        CheckedAt <= now.AddSeconds(60) &&
        CheckedAt >= now.AddMinutes(-3);
}

public interface IServiceStatusSource
{
    Task<ServiceStatusSnapshot> CheckAsync(CancellationToken ct = default);
    /// <summary>
    /// The default yields null; ServiceStatusClient returns its server-adjusted provider instead.
    /// </summary>
    TimeProvider? Clock => null;
}

public sealed class ServiceStatusClient : IServiceStatusSource
{
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly ServiceTimeProvider time;
    public TimeProvider Clock => time;

    public ServiceStatusClient(
        Uri origin,
        HttpClient http,
        TimeProvider? time = null)
    {
        // Only a bare https origin with root path and no query, fragment or user info is accepted.
        if (origin.Scheme != "https" ||
            origin.AbsolutePath != "/" ||
            origin.Query.Length != 0 ||
            origin.Fragment.Length != 0 ||
            origin.UserInfo.Length != 0)
            throw new ArgumentException(
                "A fixed HTTPS origin is required.",
                nameof(origin));

        this.http = http;
        this.time = new(time ?? TimeProvider.System);
        endpoint = new(origin, "/health/status");
    }

    public async Task<ServiceStatusSnapshot> CheckAsync(
        CancellationToken ct = default)
    {
        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on the caller's token or after twelve seconds, covering both
        // the send and the body read.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        using HttpRequestMessage request =
            new(HttpMethod.Get, endpoint);
        request.Headers.CacheControl = new()
        {
            NoCache = true,
            NoStore = true
        };
        using HttpResponseMessage response =
            await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
        // A final request URI other than the endpoint, such as one reached through a redirect, is
        // refused, and so is any Content-Encoding, so the bytes counted below are the JSON itself.
        if (response.StatusCode != HttpStatusCode.OK ||
            response.RequestMessage?.RequestUri != endpoint ||
            response.Content.Headers.ContentEncoding.Count != 0)
            throw new HttpRequestException(
                "Service check unavailable.");
        if (response.Content.Headers.ContentLength > 2_048)
            throw new InvalidDataException("Status size limit.");
        await using Stream stream =
            await response.Content.ReadAsStreamAsync(
                deadline.Token).ConfigureAwait(false);
        // One byte more than the limit: a body of 2,049 bytes or more fills the buffer and trips
        // the check below even without Content-Length.
        var bytes = new byte[2_049];
        int count = 0;
        while (count < bytes.Length)
        {
            int read = await stream.ReadAsync(
                bytes.AsMemory(count),
                deadline.Token).ConfigureAwait(false);
            if (read == 0) break;
            count += read;
        }
        if (count > 2_048)
            throw new InvalidDataException("Status size limit.");
        using JsonDocument document =
            JsonDocument.Parse(bytes.AsMemory(0, count));
        JsonElement root = document.RootElement;
        // Sorted names must equal exactly these five, so a missing, extra or repeated property
        // fails; a non-integer schema makes GetInt32 throw.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject()
                .Select(p => p.Name)
                .Order()
                .SequenceEqual(
                    ["api", "catalog", "checkedAt", "schema", "storage"]) ||
            root.GetProperty("schema").GetInt32() != 1)
            throw new InvalidDataException("Invalid status.");
        ServiceStatusSnapshot snapshot = new(
            root.GetProperty("checkedAt").GetDateTimeOffset(),
            root.GetProperty("api").GetString()!,
            root.GetProperty("catalog").GetString()!,
            root.GetProperty("storage").GetString()!);
        // Observed before the freshness test, so the server's Date header defines now for this
        // same response.
        time.Observe(response.Headers);
        // Beyond the allowed words, the states must agree: api unavailable needs catalog
        // unavailable and storage unchecked; api available forbids catalog unavailable, pairs
        // catalog available with checked storage, and pairs missing or expired catalog with
        // storage unchecked.
        if (!snapshot.IsFresh(time.GetUtcNow()) ||
            snapshot.Api is not "available" and not "unavailable" ||
            snapshot.Catalog is not
                "available" and not "missing" and not "expired" and
                not "unavailable" ||
            snapshot.Storage is
                not "available" and not "unavailable" and not "unchecked" ||
            (snapshot.Api == "unavailable" &&
             (snapshot.Catalog != "unavailable" ||
              snapshot.Storage != "unchecked")) ||
            (snapshot.Api == "available" &&
             (snapshot.Catalog == "unavailable" ||
              (snapshot.Catalog == "available" &&
               snapshot.Storage == "unchecked") ||
              (snapshot.Catalog != "available" &&
               snapshot.Storage != "unchecked"))))
            throw new InvalidDataException("Invalid or stale status.");
        return snapshot;
    }
}

/// <summary>
/// Overrides only the wall clock; timestamps, frequency, time zone and timers pass through to the
/// wrapped provider.
/// </summary>
internal sealed class ServiceTimeProvider : TimeProvider
{
    private readonly TimeProvider local;
    private readonly object gate = new();
    private DateTimeOffset? serverUtc;
    private long observedAt;

    public ServiceTimeProvider(TimeProvider local) => this.local = local;
    public bool Synchronized
    {
        get { lock (gate) return serverUtc is not null; }
    }

    public override DateTimeOffset GetUtcNow()
    {
        // With a sample, returns server time plus local time elapsed since it was taken, so Date
        // 10:00:00 observed 5 seconds ago yields 10:00:05; before any sample it is the local
        // clock.
        lock (gate)
            return serverUtc is { } now
                ? now + local.GetElapsedTime(observedAt)
                : local.GetUtcNow();
    }
    public override long GetTimestamp() => local.GetTimestamp();
    public override long TimestampFrequency => local.TimestampFrequency;
    public override TimeZoneInfo LocalTimeZone => local.LocalTimeZone;
    public override ITimer CreateTimer(
        TimerCallback callback,
        object? state,
        TimeSpan dueTime,
        TimeSpan period) =>
        local.CreateTimer(callback, state, dueTime, period);

    public void Observe(HttpResponseHeaders headers)
    {
        if (headers.Date is not { } date)
            return;
        TimeSpan age = headers.Age ?? TimeSpan.Zero;
        // A negative Age, an Age over 365 days, a year before 2020 or an overflowing sum is
        // ignored and the previous sample kept; otherwise Date plus Age replaces it.
        if (age < TimeSpan.Zero ||
            age > TimeSpan.FromDays(365) ||
            date.Year < 2020 ||
            date > DateTimeOffset.MaxValue - age)
            return;
        lock (gate)
        {
            serverUtc = date + age;
            observedAt = local.GetTimestamp();
        }
    }
}
