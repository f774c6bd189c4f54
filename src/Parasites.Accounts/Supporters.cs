/*
 * Downloads the supporter credits as JSON and keeps the last valid snapshot with its ETag.
 * RefreshAsync sends If-None-Match when it has an ETag and returns the cached snapshot on 304.
 * Otherwise it reads at most 131,072 bytes, deserializes with web defaults and validates every
 * entry before replacing the cache.
 */
namespace Parasites.Accounts;

using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

public sealed record SupporterCredit(string Tier, string Name);

public sealed record SupporterSnapshot(
    SupporterCredit[] Entries,
    DateTimeOffset? UpdatedAt);

public sealed class SupportersClient
{
    private readonly Uri address;
    private readonly HttpClient http;
    private SupporterSnapshot? cached;
    private EntityTagHeaderValue? etag;

    public SupportersClient(Uri origin, HttpClient http)
    {
        if (origin.Scheme != "https" ||
            origin.AbsolutePath != "/" ||
            origin.UserInfo.Length > 0 ||
            origin.Query.Length > 0 ||
            origin.Fragment.Length > 0)
            throw new ArgumentException("A fixed HTTPS origin is required.");
        address = new(origin, "v1/supporters");
        this.http = http;
    }

    public async Task<SupporterSnapshot> RefreshAsync(
        CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, address);
        request.Headers.Accept.ParseAdd("application/json");
        if (etag is not null) request.Headers.IfNoneMatch.Add(etag);
        using HttpResponseMessage response =
            await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);
        // A 304 with nothing cached falls through to the status check below and throws.
        if (response.StatusCode == HttpStatusCode.NotModified &&
            cached is not null) return cached;
        if (response.StatusCode != HttpStatusCode.OK ||
            response.Content.Headers.ContentLength > 131_072)
            throw new IOException("Credits unavailable.");
        await using Stream stream =
            await response.Content.ReadAsStreamAsync(ct)
                .ConfigureAwait(false);
        using MemoryStream bytes = new();
        byte[] buffer = new byte[8192];
        for (int read;
            (read = await stream.ReadAsync(buffer, ct)
                .ConfigureAwait(false)) > 0;)
        {
            // Checked before each write, so the body stays within 131,072 bytes even without
            // Content-Length.
            if (bytes.Length + read > 131_072)
                throw new IOException("Credits too large.");
            bytes.Write(buffer, 0, read);
        }
        SupporterSnapshot? snapshot = JsonSerializer
            .Deserialize<SupporterSnapshot>(
                bytes.ToArray(),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The whole list is rejected for over 5,000 entries, a tier other than alpha or beta, a
        // blank name, a name over 80 chars, a control char or one in U+202A–U+202E or
        // U+2066–U+2069, an UpdatedAt over five minutes past local UTC, or entries without
        // UpdatedAt.
        if (snapshot?.Entries is null ||
            snapshot.Entries.Length > 5_000 ||
            snapshot.Entries.Any(v => v is null ||
                v.Tier != "alpha" && v.Tier != "beta" ||
                string.IsNullOrWhiteSpace(v.Name) ||
                v.Name.Length > 80 ||
                v.Name.Any(c =>
                    char.IsControl(c) ||
                    c is >= '\u202A' and <= '\u202E' or
                        '\u2066' or '\u2067' or
                        '\u2068' or '\u2069')) ||
            (snapshot.UpdatedAt is { } at &&
             at > DateTimeOffset.UtcNow.AddMinutes(5)) ||
            (snapshot.Entries.Length != 0 && snapshot.UpdatedAt is null))
            throw new IOException("Invalid credits.");
        // Cache and ETag change only after validation; a 200 without an ETag clears it, so the
        // next request is unconditional.
        cached = snapshot;
        etag = response.Headers.ETag;
        return cached;
    }
}
