/*
 * Reads one news post that a verified catalog links to. The link must be an HTTPS address on the
 * catalog's own origin, the response is not followed through redirects, is bounded in size, and
 * its title and body pass the same display-text checks as catalog news.
 */
using System.Net;
using System.Text.Json;
using Parasites.PatchCore;
using Parasites.PatchCore.Distribution;

namespace Parasites.Accounts;

public sealed record PublicNewsPost(string Id, DateTimeOffset PublishedAt, string Title, string Body);

public sealed class NewsPostClient(Uri origin, HttpClient http)
{
    const long Limit = 262144;

    public async Task<PublicNewsPost> ReadAsync(string url, CancellationToken ct)
    {
        if (url.Length > 2048 || url.Any(char.IsControl) || !Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != "https" ||
            address.UserInfo.Length != 0 || address.Fragment.Length != 0 || address.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority))
            throw new InvalidDataException("News link is not on the catalog origin.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri != address || response.Content.Headers.ContentLength > Limit)
            throw new HttpRequestException("News post unavailable.");
        var bytes = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
        if (bytes.Length > Limit) throw new InvalidDataException("News post size limit.");
        ManifestJson.CheckJson(bytes, (int)Limit);
        var post = JsonSerializer.Deserialize<PublicNewsPost>(bytes, ManifestJson.Options) ?? throw new InvalidDataException("Missing news post.");
        if (!ManifestValidator.IsReleaseId(post.Id) || post.PublishedAt == default) throw new InvalidDataException("Invalid news post.");
        CatalogFormat.Text(post.Title, 200); CatalogFormat.Text(post.Body, 16000);
        return post;
    }
}
