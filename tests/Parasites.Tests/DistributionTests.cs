/*
 * Checks the signed release catalog and the release download client. Catalogs are signed either
 * with the publisher's release key, which ReleaseTrust accepts, or with a freshly generated P-256
 * key it does not; CatalogClient must verify, cache, localize and refuse a lower revision, and
 * must only read linked posts on its configured origin. ReleaseDownloadClient must reject
 * manifests that fail the trust check or disagree with their catalog entry, and channel replies
 * whose flags contradict each other.
 */
using System.Security.Cryptography;
using Parasites.Accounts;
using Parasites.PatchCore.Distribution;

namespace Parasites.Tests;

public sealed class DistributionTests
{
    /// <summary>
    /// Builds a catalog document with schema 1, a fixed product id, the given revision, issued now
    /// and expiring in 30 days, plus one news item titled in en-US and de-DE but summarised only in
    /// en-US, linked under the service origin.
    /// </summary>
    static ReleaseCatalog Catalog(long revision, params ReleaseInfo[] releases)
    {
        var now = DateTimeOffset.UtcNow;
        return new ReleaseCatalog(1, ReleaseCatalog.DocumentKind, "the-parasites", revision, now, now.AddDays(30), releases,
            [new NewsInfo("n1", now, new() { ["en-US"] = "Out now", ["de-DE"] = "Jetzt da" }, new() { ["en-US"] = "Short" }, TestService.Origin + "news/n1")], new CatalogAppearance());
    }

    [Fact]
    public async Task Catalog_refresh_verifies_caches_localizes_and_reads_linked_news()
    {
        using var service = new TestService();
        var release = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "one")), 1, DateTimeOffset.UtcNow);
        // The catalog is signed under key id "stub-release" anew on every request.
        service.Routes["GET /v1/catalog"] = _ => TestService.Bytes(CatalogFormat.Sign(Catalog(5, release.Info), "stub-release", service.Publisher.ReleaseKey));
        service.Routes["GET /news/n1"] = _ => TestService.Json(new { id = "n1", publishedAt = DateTimeOffset.UtcNow, title = "Out now", body = "The full post." });
        var cache = Path.Combine(service.Folder, "catalog.signed.json");

        // The cache path is passed in, so the verified document is stored there for later offline
        // use.
        var snapshot = await new CatalogClient(TestService.Origin, service.Http(), service.ReleaseTrust, cache).RefreshAsync();
        Assert.Equal(["release-1"], snapshot.Catalog.Releases.Select(r => r.Id));
        var news = snapshot.Catalog.News.Single();
        // Localize returns the requested language when present and falls back otherwise: de-DE
        // gives "Jetzt da", while fr-FR, absent, gives the en-US "Out now".
        Assert.Equal(("Jetzt da", "Out now"), (CatalogFormat.Localize(news.Title, "de-DE"), CatalogFormat.Localize(news.Title, "fr-FR")));

        // No refresh is called on this client, so Cached must already be filled from the cache
        // file at construction and flagged FromCache.
        var offline = new CatalogClient(TestService.Origin, service.Http(), service.ReleaseTrust, cache);
        Assert.True(offline.Cached!.FromCache);
        Assert.Equal("The full post.", (await offline.ReadLinkedPostAsync(news.Url!, default)).Body);
        // A post URL on another host is refused with InvalidDataException even though its path
        // matches.
        await Assert.ThrowsAsync<InvalidDataException>(() => offline.ReadLinkedPostAsync("https://elsewhere.test/news/n1", default));
    }

    [Fact]
    public async Task Catalog_with_untrusted_signature_or_older_revision_is_refused()
    {
        using var service = new TestService();
        var cache = Path.Combine(service.Folder, "catalog.signed.json");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        service.Routes["GET /v1/catalog"] = _ => TestService.Bytes(CatalogFormat.Sign(Catalog(5), "stub-release", other));
        var client = new CatalogClient(TestService.Origin, service.Http(), service.ReleaseTrust, cache);
        await Assert.ThrowsAsync<CryptographicException>(() => client.RefreshAsync());
        // A signature from an untrusted key fails with CryptographicException and leaves no cache
        // file behind.
        Assert.False(File.Exists(cache));

        service.Routes["GET /v1/catalog"] = _ => TestService.Bytes(CatalogFormat.Sign(Catalog(5), "stub-release", service.Publisher.ReleaseKey));
        await client.RefreshAsync();
        // Revision 4 after an accepted revision 5 is refused as a rollback, and a fresh client
        // reading the cache still sees revision 5.
        service.Routes["GET /v1/catalog"] = _ => TestService.Bytes(CatalogFormat.Sign(Catalog(4), "stub-release", service.Publisher.ReleaseKey));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.RefreshAsync());
        Assert.Equal(5, new CatalogClient(TestService.Origin, service.Http(), service.ReleaseTrust, cache).Cached!.Catalog.Revision);
    }

    [Fact]
    public async Task Release_manifest_must_be_trusted_and_match_the_catalog()
    {
        using var service = new TestService();
        var release = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "one")), 1, DateTimeOffset.UtcNow);
        service.ServeReleases(release);
        using var account = await service.SignedInAsync();
        Assert.Equal("release-1", (await service.Downloads(account).GetReleaseAsync(release.Info)).Manifest.ReleaseId);
        // Altering only FullBytes in the catalog entry makes it disagree with the fetched
        // manifest, which is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.Downloads(account).GetReleaseAsync(release.Info with { FullBytes = 1 }));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This client trusts only an unrelated key, so manifest verification fails with some
        // CryptographicException subtype, hence ThrowsAnyAsync.
        var untrusted = new ReleaseDownloadClient(TestService.Origin, service.Http(), account, Parasites.Stubs.Publisher.Trust(other, "stub-release"));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => untrusted.GetReleaseAsync(release.Info));
    }

    [Fact]
    public async Task Channel_access_reads_beta_and_rejects_privilege_without_beta()
    {
        using var service = new TestService();
        using var account = await service.SignedInAsync();
        service.Routes["GET /v1/channels"] = _ => TestService.Json(new { channels = new[] { "stable", "beta" } });
        Assert.Equal((true, true), await service.Downloads(account).GetChannelAccessAsync());
        // A reply claiming privileged access without listing "beta" is rejected as inconsistent.
        service.Routes["GET /v1/channels"] = _ => TestService.Json(new { channels = new[] { "stable" }, privileged = true });
        await Assert.ThrowsAsync<InvalidDataException>(() => service.Downloads(account).GetChannelAccessAsync());
    }
}
