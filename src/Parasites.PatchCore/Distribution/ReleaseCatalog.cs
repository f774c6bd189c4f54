/*
 * Immutable records hold a channel's release catalog as deserialised data, and only two members
 * compute anything. ReleaseInfo.DownloadAvailable treats a null DownloadUntil as no expiry and
 * otherwise requires now to be strictly before it, so at the exact expiry instant the package
 * counts as unavailable. ReleaseCatalog.Latest keeps releases whose Channel equals the argument by
 * ordinal, case-sensitive comparison and picks the highest Sequence, not the latest PublishedAt.
 * With no match MaxBy yields null, and when Sequence values tie the earliest one in array order
 * wins, so sequences 3, 7, 7 return the first 7.
 */
namespace Parasites.PatchCore.Distribution;

using System.Linq;

/// <summary>
/// Maps localised by culture. Any <c>CultureInfo.CurrentCulture.Name</c> (ru-RU, en-US,
/// ja-JP) first, then the two-letter language (ru, en); if both are absent — the English
/// text or the entry alone.
/// </summary>
public sealed record ReleaseInfo(
    string Id,
    string Version,
    string Channel,
    long Sequence,
    string Fingerprint,
    long FullBytes,
    DateTimeOffset PublishedAt,
    Dictionary<string, string> Notes,
    DateTimeOffset? DownloadUntil = null)
{
    /// <summary>The full package is published and is not past download expiry.</summary>
    public bool DownloadAvailable(DateTimeOffset now) =>
        DownloadUntil is not { } until || now < until;
}

/// <summary>
/// Title and Body are separate culture-keyed maps, so a culture can appear in one and be missing
/// from the other. Url defaults to null for items that have no link.
/// </summary>
public sealed record NewsInfo(
    string Id,
    DateTimeOffset PublishedAt,
    Dictionary<string, string> Title,
    Dictionary<string, string> Body,
    string? Url = null);

/// <summary>
/// The home magazine's presentation: the accent of the announcements screen (hex,
/// written verbatim into the stylesheet — admin-chosen, the FeaturePlane rule holds:
/// rich text is admin-authored) and the background opacity. Absent in a catalog =
/// the screen keeps its stylesheet defaults.
/// </summary>
public sealed record CatalogAppearance(string Accent = "#E8CD48", double BackgroundOpacity = 0.09);

/// <summary>
/// The per-channel release document (<c>releases/catalog.json</c>): every version the
/// channel has ever published with its delta links, the newest are the fresh ones.
/// </summary>
public sealed record ReleaseCatalog(
    int Schema,
    string Kind,
    string Product,
    long Revision,
    DateTimeOffset GeneratedAt,
    DateTimeOffset ExpiresAt,
    ReleaseInfo[] Releases,
    NewsInfo[] News,
    CatalogAppearance? Appearance)
{
    /// <summary>The kind the document declares about itself (v0.6.21: the release document
    /// grew news) — readers refuse anything else, never guessing at a foreign format.</summary>
    public const string DocumentKind = "parasites-release-catalog-v1";

    /// <summary>Newest release of the channel, or null when it has none (empty catalogs allowed).</summary>
    public ReleaseInfo? Latest(string channel) =>
        Releases.Where(r => r.Channel == channel).MaxBy(r => r.Sequence);
}
